/*
 * Plays a killed enemy's death animation, facing the way it was last moving, and draws it with a
 * ground shadow until the animation finishes. DyingEnemyManager keeps a list of these. On each
 * update it advances every entry and drops any whose AnimationComplete event has fired. On each
 * draw it renders only entries whose sprite bounds meet the camera's world bounds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sprites;
using TDEngine;
using Util;

namespace Collect.Gameplay
{
	class DyingEnemy
	{
		public Vector2 Location { get { return EnemySprite.Location; } }
		public bool IsComplete { get; private set; }
		public ActiveSprite EnemySprite { get { return Dying.ASprite; } }

		private readonly Vector2 HitBoxSize;
		private readonly Enemy Dying;

		public DyingEnemy(Enemy enemy)
		{
			Dying = enemy;
			setDeathAnim(enemy.Velocity);
			EnemySprite.AnimationComplete += new EventHandler(EnemySprite_AnimationComplete);
			// The bullet hit box size is captured once here and sizes the shadow for the rest of
			// the animation.
			HitBoxSize = enemy.BulletBox.Size;
		}

		private void setDeathAnim(Vector2 enemyVelocity)
		{
			string anim = "front";
			// The larger velocity axis picks the facing, and a tie goes to the vertical axis. For
			// example, velocity (3, -5) gives back-death, and zero velocity gives front-death.
			if (Math.Abs(enemyVelocity.Y) >= Math.Abs(enemyVelocity.X))
				anim = (enemyVelocity.Y < 0) ? "back" : "front";
			else
				anim = (enemyVelocity.X < 0) ? "left" : "right";
			anim += "-death";
			EnemySprite.SetAnimation(anim, true);
		}

		public void Update(ref TimeSpan ts)
		{
			EnemySprite.Update(ref ts);
			Dying.UpdateDamage(ref ts);
		}

		public void Draw(GameTime gt, CameraRenderInfo camInfo)
		{
			Vector2 camSpace = camInfo.TransformWorldLocation(Location);
			// The shadow sits half the hit box height below the sprite centre, scaled into screen
			// space by the aspect ratio's Y.
			Vector2 shadowLoc = camSpace + Vector2.UnitY * (camInfo.AspectRatio.Y * HitBoxSize.Y / 2);
			// The shadow is as wide as the hit box and flattened to 70% of that in height.
			Vector2 shadowScale = new Vector2(1, 0.7f) * (HitBoxSize.X / G.Inst.ShadowCircle.Width);
			// Squaring the sprite alpha makes the shadow fade faster than the sprite. At alpha 0.5
			// the shadow opacity is 0.28 × 0.25 = 0.07.
			camInfo.SpriteBatch.Draw(G.Inst.ShadowCircle, shadowLoc, null,
				Color.Black * (0.28f * EnemySprite.Alpha * EnemySprite.Alpha), 0,
				Utils.GetCenter(G.Inst.ShadowCircle), shadowScale * camInfo.AspectRatio, SpriteEffects.None, 0);
			EnemySprite.Draw(camInfo.SpriteBatch, camSpace,
				EnemySprite.Alpha, EnemySprite.Rotation, camInfo.AspectRatio * Dying.RenderScale);
			Dying.DrawDamage(camInfo);
		}

		void EnemySprite_AnimationComplete(object sender, EventArgs e)
		{
			IsComplete = true;
		}
	}

	class DyingEnemyManager : ICameraDrawable
	{
		readonly System.Collections.Generic.List<DyingEnemy> Dying = new System.Collections.Generic.List<DyingEnemy>();

		/// <summary>
		/// Culling happens per enemy in Draw, so the manager itself reports unbounded visibility.
		/// </summary>
		public Rectangle VisibleBounds { get { return Utils.MaxRectangle; } }

		public void AddDeadEnemy(Enemy e)
		{
			Dying.Add(new DyingEnemy(e));
		}

		public void Update(ref TimeSpan ts)
		{
			for (int i = 0; i < Dying.Count; i++)
			{
				Dying[i].Update(ref ts);
				if (Dying[i].IsComplete)
					Dying.RemoveAt(i--);
			}
		}

		public void Draw(GameTime gt, CameraRenderInfo camInfo)
		{
			for (int i = 0; i < Dying.Count; i++)
			{
				if (camInfo.WorldBounds.Intersects(Dying[i].EnemySprite.VisibleBounds))
					Dying[i].Draw(gt, camInfo);
			}
		}
	}
}
