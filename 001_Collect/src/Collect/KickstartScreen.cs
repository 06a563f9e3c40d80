/*
 * Shows a full-screen countdown to a fixed UTC end time over a background image, with a title
 * sprite that flickers between three frames. Update advances the flicker phase and Draw reads it
 * to pick a frame, while the timer is recomputed from the system clock on every draw. Any menu
 * select or cancel closes this screen and then exits the whole game.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Collect
{
	class KickstartScreen : ScreenMgmt.GameScreen
	{
		public static readonly DateTime KSEnding = new DateTime(2013, 11, 12, 22, 55, 00, DateTimeKind.Utc);

		/// <summary>
		/// Flicker phase cycling 0..3: even phases show anim0, phase 1 shows anim1 and phase 3
		/// shows anim2.
		/// </summary>
		private int animFlash = 0;
		Vector2 timerLoc = new Vector2(562, 360);
		Texture2D bgimg, anim0, anim1, anim2;
		TimeSpan flashTime = TimeSpan.FromMilliseconds(200);

		public KickstartScreen() { }

		public override void LoadContent()
		{
			bgimg = Owner.Game.Content.Load<Texture2D>("ks-screen");
			anim0 = Owner.Game.Content.Load<Texture2D>("sdm-title0");
			anim1 = Owner.Game.Content.Load<Texture2D>("sdm-title1");
			anim2 = Owner.Game.Content.Load<Texture2D>("sdm-title2");
			base.LoadContent();
		}

		public override void HandleInput(ScreenMgmt.InputState input)
		{
			PlayerIndex index;
			if(input.IsMenuCancel(this.ControllingPlayer, out index) ||
				input.IsMenuSelect(this.ControllingPlayer, out index))
			{
				this.ExitScreen();
				this.Owner.Game.Exit();
			}
			base.HandleInput(input);
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// The timer is reset to a fixed length rather than carrying over the overshoot, so
			// each phase lasts at least its nominal time. The resulting sequence is anim0 for 200
			// ms, anim1 for 75 ms, anim0 for 200 ms, anim2 for 75 ms, then repeat.
			if ((flashTime -= gameTime.ElapsedGameTime) <= TimeSpan.Zero)
			{
				animFlash = (animFlash + 1) % 4;
				flashTime = (animFlash % 2 == 0) ? TimeSpan.FromMilliseconds(200) : TimeSpan.FromMilliseconds(75);
			}
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		public override void Draw(GameTime gameTime)
		{
			Texture2D animTex = (animFlash % 2 == 0) ? anim0 : (animFlash == 1 ? anim1 : anim2);
			TimeSpan diff = KSEnding - DateTime.UtcNow;
			// Days are truncated from the total and the rest are components, so 1 day 2 h 3 min 4
			// s left gives "01:02:03:04". Once the end time has passed, the difference is negative
			// and the fields go negative.
			int days = (int)diff.TotalDays;
			int hours = diff.Hours;
			int min = diff.Minutes;
			int sec = diff.Seconds;
			string str = string.Format("{0:00}:{1:00}:{2:00}:{3:00}", days, hours, min, sec);
			Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
			Owner.SpriteBatch.Draw(bgimg, Vector2.Zero, Color.White);
			Owner.SpriteBatch.Draw(animTex, new Vector2(878, 087), Color.White);
			Owner.SpriteBatch.DrawString(Owner.Font, str, timerLoc, Color.White, 0, Util.Utils.GetCenter(Owner.Font, str), 2, SpriteEffects.None, 0);
			Owner.SpriteBatch.End();
			base.Draw(gameTime);
		}
	}
}
